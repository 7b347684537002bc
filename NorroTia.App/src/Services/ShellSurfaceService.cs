/*
 * Opens Windows shell surfaces (Start, Quick Settings, the input-method flyout, Task View, the
 * quick-link menu, the shutdown dialog and show-desktop) by trying methods in turn. These are
 * Shell.Application COM calls, native commands from ShellSurfaceNativeMethods, UI Automation
 * presses on taskbar buttons, and finally a native fallback after held modifiers are released or a
 * shell-executed settings URI. Start, Quick Settings and the keyboard-driven surfaces first await
 * RevealTaskbarAsync, abort when the reveal reports not ready, and dispose it when done. Each
 * surface family claims an int flag with Interlocked.CompareExchange, so an overlapping request
 * returns success at once. A background watcher stamps when Quick Settings leaves the foreground,
 * and a request arriving right after that is ignored.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using NorroTia.App.Interop;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace NorroTia.App.Services;

/// <summary>
/// Names the native Windows 11 shell surfaces and opens them.
/// </summary>
internal static class ShellSurfaceService
{
    /// <summary>
    /// Each _opening flag is 0 when idle and 1 while a request of its kind runs; it is claimed by
    /// CompareExchange and reset with Volatile.Write in a finally block. _openingTray is shared by
    /// Quick Settings and the other tray surfaces.
    /// </summary>
    private static int _openingTray;
    private static int _openingKeyboardSurface;
    private static int _openingStart;
    private static int _openingShutdownDialog;
    /// <summary>
    /// Set to 1 while the single Quick Settings watcher task is polling.
    /// </summary>
    private static int _watchingQuickSettings;
    /// <summary>
    /// Environment.TickCount64 in milliseconds when the watcher last finished; it stays 0 until a
    /// watcher has run.
    /// </summary>
    private static long _quickSettingsClosedAt;
    private const long RecentCloseMs = 400;

    /// <summary>Reveals the hidden taskbar for native shell UI when enabled.</summary>
    internal static Func<Task<Taskbar.TaskbarFullHideController.Reveal?>>? PrepareTaskbar { get; set; }

    /// <summary>Reveals the taskbar through <see cref="PrepareTaskbar"/>, or yields no reveal.</summary>
    internal static Task<Taskbar.TaskbarFullHideController.Reveal?> RevealTaskbarAsync() =>
        PrepareTaskbar?.Invoke() ?? Task.FromResult<Taskbar.TaskbarFullHideController.Reveal?>(null)!;

    /// <summary>Makes the hidden taskbar accept input without showing it, when enabled.</summary>
    internal static Func<Task<Taskbar.TaskbarFullHideController.Reveal?>>? PrepareHiddenTaskbarInput { get; set; }

    /// <summary>Prepares hidden taskbar input through <see cref="PrepareHiddenTaskbarInput"/>, or yields no reveal.</summary>
    internal static Task<Taskbar.TaskbarFullHideController.Reveal?> PrepareHiddenTaskbarInputAsync() =>
        PrepareHiddenTaskbarInput?.Invoke() ?? Task.FromResult<Taskbar.TaskbarFullHideController.Reveal?>(null)!;

    /// <summary>
    /// Toggles the desktop like Win+D through the Shell.Application automation
    /// object; the native shell command is the fallback.
    /// </summary>
    internal static async Task<bool> ToggleDesktopAsync()
    {
        // Only COM, invocation and cast failures are absorbed here; any other exception propagates
        // to the caller.
        try
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            // When the ProgID is not registered or no instance is created, control falls through
            // to the native fallback; the COM object is released even if the call throws.
            if (type is not null) if (Activator.CreateInstance(type) is { } shell) try
            {
                _ = type.InvokeMember("ToggleDesktop", System.Reflection.BindingFlags.InvokeMethod, null, shell, null);
                return true;
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        catch (Exception ex) when (ex is COMException or System.Reflection.TargetInvocationException or InvalidCastException)
        {
            // Some sessions do not expose Shell.Application through automation;
            // the native shell command remains the fallback.
        }

        // Reached when automation was unavailable or failed; ShowDesktop goes through the
        // modifier-release wait.
        return await RunWhenModifiersReleasedAsync(ShellSurfaceNativeMethods.ShowDesktop);
    }

    /// <summary>
    /// Opens Start. The taskbar command is tried first, then the Start button
    /// through UI Automation, then the native fallback. An elevated taskbar or
    /// foreground window is reported instead of being worked around.
    /// </summary>
    internal static async Task<ShellSurfaceResult> OpenStartMenuAsync()
    {
        // A call made while another is running reports Opened at once and touches nothing.
        if (Interlocked.CompareExchange(ref _openingStart, 1, 0) != 0) return ShellSurfaceResult.Opened;
        try
        {
            // A null reveal is treated as nothing to wait for; only a reveal reporting Ready false
            // aborts. The reveal stays alive for the whole attempt and is disposed when the method
            // leaves.
            using var reveal = await RevealTaskbarAsync();
            if (reveal is { Ready: false }) return ShellSurfaceResult.Failed;
            if (ShellSurfaceNativeMethods.PostStartMenuCommand())
            {
                // Polls up to 16 times at 50 ms, about 800 ms, for Start to take the foreground
                // after the posted command.
                for (var check = 0; check < 16; check++)
                {
                    await Task.Delay(50);
                    if (ShellSurfaceNativeMethods.IsStartMenuForeground()) return ShellSurfaceResult.Opened;
                }
            }

            // Checked again when the post failed, in case Start is already up.
            if (ShellSurfaceNativeMethods.IsStartMenuForeground()) return ShellSurfaceResult.Opened;
            // UI Automation on the Start button is skipped when the taskbar runs elevated.
            if (!ShellSurfaceNativeMethods.IsTaskbarElevated())
            {
                var (invoked, alreadyOpen) = await Task.Run(TryInvokeStartButton);
                if (alreadyOpen || ShellSurfaceNativeMethods.IsStartMenuForeground()) return ShellSurfaceResult.Opened;
                if (invoked)
                {
                    // Give Start time to become foreground after the invocation.
                    for (var check = 0; check < 12; check++)
                    {
                        await Task.Delay(50);
                        if (ShellSurfaceNativeMethods.IsStartMenuForeground()) return ShellSurfaceResult.Opened;
                    }

                    // When Start did not take the foreground within about 600 ms, a Start button
                    // whose toggle state is On still counts as opened.
                    if (await Task.Run(IsStartButtonToggledOn)) return ShellSurfaceResult.Opened;
                }
            }

            // Elevation is reported before the native fallback is tried. After a failed fallback
            // it is checked again, so Failed is returned only when neither window is elevated.
            if (ShellSurfaceNativeMethods.IsTaskbarElevated() || ShellSurfaceNativeMethods.IsForegroundElevated()) return ShellSurfaceResult.ElevatedForeground;
            return await RunWhenModifiersReleasedAsync(ShellSurfaceNativeMethods.OpenStartMenu)
                ? ShellSurfaceResult.Opened
                : (ShellSurfaceNativeMethods.IsTaskbarElevated() || ShellSurfaceNativeMethods.IsForegroundElevated()
                    ? ShellSurfaceResult.ElevatedForeground : ShellSurfaceResult.Failed);
        }
        finally { Volatile.Write(ref _openingStart, 0); }
    }

    internal static Task<ShellSurfaceResult> OpenQuickLinkMenuAsync() => OpenKeyboardSurfaceAsync(ShellSurfaceNativeMethods.OpenQuickLinkMenu);
    internal static Task<ShellSurfaceResult> OpenTaskViewAsync() => OpenKeyboardSurfaceAsync(ShellSurfaceNativeMethods.OpenTaskView);

    /// <summary>
    /// Opens the native shutdown dialog through the Shell.Application
    /// ShutdownWindows command. There is no keystroke fallback.
    /// </summary>
    internal static async Task<bool> OpenShutdownDialogAsync()
    {
        // Overlapping calls return true without opening a second dialog.
        if (Interlocked.CompareExchange(ref _openingShutdownDialog, 1, 0) != 0) return true;
        try
        {
            // COM creation and the call run on a pool thread. Every exception except
            // OutOfMemoryException becomes false, and a created COM object is released on every
            // path.
            return await Task.Run(() =>
            {
                object? shell = null;
                try
                {
                    var type = Type.GetTypeFromProgID("Shell.Application");
                    if (type is null || (shell = Activator.CreateInstance(type)) is null) return false;
                    _ = type.InvokeMember("ShutdownWindows", System.Reflection.BindingFlags.InvokeMethod, null, shell, null);
                    return true;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
                finally { if (shell is not null) Marshal.FinalReleaseComObject(shell); }
            });
        }
        finally { Volatile.Write(ref _openingShutdownDialog, 0); }
    }

    private static async Task<ShellSurfaceResult> OpenKeyboardSurfaceAsync(Func<bool> open)
    {
        // One flag covers both Task View and the quick-link menu, so a request for either while
        // the other is opening returns Opened without acting.
        if (Interlocked.CompareExchange(ref _openingKeyboardSurface, 1, 0) != 0) return ShellSurfaceResult.Opened;
        try
        {
            // Checked before the reveal, so an elevated foreground never triggers a taskbar
            // reveal.
            if (ShellSurfaceNativeMethods.IsForegroundElevated()) return ShellSurfaceResult.ElevatedForeground;
            using var reveal = await RevealTaskbarAsync();
            if (reveal is { Ready: false }) return ShellSurfaceResult.Failed;
            return await RunWhenModifiersReleasedAsync(open) ? ShellSurfaceResult.Opened : ShellSurfaceResult.Failed;
        }
        finally { Volatile.Write(ref _openingKeyboardSurface, 0); }
    }

    private static async Task<bool> RunWhenModifiersReleasedAsync(Func<bool> action)
    {
        // Give the user's physical modifier keys a short, bounded chance to be
        // released before the action runs; while one is still held the action
        // is skipped.
        for (var attempt = 0; attempt < 10 && ShellSurfaceNativeMethods.HasHeldModifier(); attempt++)
            await Task.Delay(50);
        // After up to 10 waits of 50 ms, about 500 ms, a still-held modifier makes this return
        // true without calling the action; otherwise the action's own result is returned.
        return ShellSurfaceNativeMethods.HasHeldModifier() || action();
    }

    /// <summary>Opens Windows 11 Quick Settings, or closes it when it is in the foreground.</summary>
    internal static async Task<bool> OpenQuickSettingsAsync(string fallbackUri)
    {
        // Below build 22000 the plain tray-button path is used, which takes the same _openingTray
        // lock itself.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return await OpenTraySurfaceAsync(IsQuickSettingsButton, fallbackUri);
        // Because the lock is shared with OpenTraySurfaceAsync, a Quick Settings request and an
        // input-method request never run together.
        if (Interlocked.CompareExchange(ref _openingTray, 1, 0) != 0) return true;
        try
        {
            using var reveal = await RevealTaskbarAsync();
            // If the taskbar cannot be revealed, the settings page at fallbackUri opens instead.
            if (reveal is { Ready: false }) return OpenSettings(fallbackUri);
            return await Task.Run(async () =>
            {
                // When Quick Settings already holds the foreground, the request closes it, giving
                // toggle behaviour.
                if (ShellSurfaceNativeMethods.IsQuickSettingsForeground())
                {
                    ShellSurfaceNativeMethods.CloseQuickSettings();
                    return true;
                }

                // Ignore a request that arrives right after a Quick Settings
                // surface opened here was closed.
                if (Environment.TickCount64 - Interlocked.Read(ref _quickSettingsClosedAt) < RecentCloseMs) return true;

                // Prefer the explicit command; the tray button is used only
                // when that command is unavailable or rejected.
                if (!ShellSurfaceNativeMethods.IsForegroundElevated() && ShellSurfaceNativeMethods.OpenQuickSettings())
                {
                    // If the command succeeds but Quick Settings does not show within about a
                    // second, control falls through to the final check below.
                    if (await WaitForQuickSettingsAsync()) return true;
                }
                else
                {
                    // stillWanted skips the press when Quick Settings has meanwhile opened, so an
                    // open surface is not pressed again. A skipped press still counts as invoked
                    // and is then confirmed by the wait.
                    var invoked = TryInvokeTrayButton(IsQuickSettingsButton, () => !IsQuickSettingsOpen());
                    if (invoked) invoked = await WaitForQuickSettingsAsync();
                    if (invoked) return true;
                }

                // Last resort: a surface that opened late still counts; otherwise the settings URI
                // opens.
                return IsQuickSettingsOpen() || OpenSettings(fallbackUri);
            });
        }
        finally { Volatile.Write(ref _openingTray, 0); }
    }

    internal static Task<bool> OpenInputMethodAsync() => OpenTraySurfaceAsync(IsInputMethodButton, "ms-settings:keyboard");
    internal static bool OpenInputMethodSettings() => OpenSettings("ms-settings:keyboard");
    internal static bool OpenSystemSettings(string uri) => OpenSettings(uri);

    /// <summary>
    /// Either the automation id or the class name alone is enough to match.
    /// </summary>
    internal static bool IsStartButton(string? id, string? className) => id == "StartButton" || className == "Start";

    internal static bool IsQuickSettingsButton(string? id, string? className, string? name) =>
        // Only SystemTray's omni buttons represent the Windows 11 Quick
        // Settings control.
        id == "SystemTrayIcon" && (className is "SystemTray.OmniButton" or "SystemTray.OmniButtonCenter");

    /// <summary>
    /// Matches by automation id only; class name and name are not consulted.
    /// </summary>
    internal static bool IsInputMethodButton(string? id, string? className, string? name) =>
        id == "InputIndicatorButton";

    /// <summary>
    /// The `or` pattern applies to processName alone, so both the control-center identity and a
    /// ShellHost or ShellExperienceHost owner are required.
    /// </summary>
    internal static bool IsQuickSettingsSurface(string? id, string? className, string processName)
        => (id == "ControlCenterRegion" || className == "ControlCenterWindow")
           && processName is "ShellHost" or "ShellExperienceHost";

    /// <summary>
    /// Polls up to 10 times at 100 ms, about one second; on success it starts the close watcher.
    /// </summary>
    private static async Task<bool> WaitForQuickSettingsAsync()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(100);
            if (IsQuickSettingsOpen())
            {
                WatchQuickSettings();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any one of three signals holds: foreground, visible, or UI Automation focus inside
    /// the control center.
    /// </summary>
    private static bool IsQuickSettingsOpen()
        => ShellSurfaceNativeMethods.IsQuickSettingsForeground()
           || ShellSurfaceNativeMethods.IsQuickSettingsVisible()
           || IsQuickSettingsFocused();

    private static void WatchQuickSettings()
    {
        // Only one watcher runs at a time; a second call while it polls returns at once.
        if (Interlocked.CompareExchange(ref _watchingQuickSettings, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Polls every 100 ms while Quick Settings stays in the foreground, capped at 3000
                // checks, about five minutes.
                for (var check = 0; check < 3000 && ShellSurfaceNativeMethods.IsQuickSettingsForeground(); check++)
                    await Task.Delay(100);
                // The close time is stamped whether the loop ended by a close or by the cap. The
                // 400 ms check in OpenQuickSettingsAsync reads it.
                Interlocked.Exchange(ref _quickSettingsClosedAt, Environment.TickCount64);
            }
            finally { Volatile.Write(ref _watchingQuickSettings, 0); }
        });
    }

    private static bool IsQuickSettingsFocused()
    {
        try
        {
            var depth = 0;
            // Walks up from the focused element through at most 12 elements of the raw tree,
            // stopping early when GetParent returns null at the root.
            for (var item = AutomationElement.FocusedElement; item is not null && depth < 12; item = TreeWalker.RawViewWalker.GetParent(item), depth++)
            {
                var current = item.Current;
                // Treat the focus chain as Quick Settings only when the
                // enclosing control-center identity is part of it.
                if (current.AutomationId != "ControlCenterRegion" && current.ClassName != "ControlCenterWindow") continue;
                // The first control-center element on the chain decides the result; if it is
                // offscreen, Quick Settings counts as not open.
                if (current.IsOffscreen) return false;
                // A process that has already exited makes GetProcessById throw ArgumentException,
                // which the filter below catches.
                using var process = Process.GetProcessById(current.ProcessId);
                return IsQuickSettingsSurface(current.AutomationId, current.ClassName, process.ProcessName);
            }
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
            or COMException or ArgumentException or Win32Exception) { }
        // Also reached when no control-center element lies within 12 levels, or when an automation
        // or process lookup failed.
        return false;
    }

    private static async Task<bool> OpenTraySurfaceAsync(Func<string?, string?, string?, bool> matches, string fallbackUri)
    {
        if (Interlocked.CompareExchange(ref _openingTray, 1, 0) != 0) return true;
        try
        {
            // The button search runs on a pool thread; when no matching button was pressed,
            // fallbackUri opens.
            return await Task.Run(() => TryInvokeTrayButton(matches)) || OpenSettings(fallbackUri);
        }
        finally { Volatile.Write(ref _openingTray, 0); }
    }

    private static AutomationElement? FindStartButtonElement()
    {
        // Searches only the desktop root's direct children for the taskbar window class, then
        // scans every descendant button; disabled Start buttons are skipped.
        var taskbar = AutomationElement.RootElement.FindFirst(TreeScope.Children,
            new PropertyCondition(AutomationElement.ClassNameProperty, "Shell_TrayWnd"));
        if (taskbar is null) return null;
        foreach (AutomationElement button in taskbar.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
        {
            var info = button.Current;
            if (IsStartButton(info.AutomationId, info.ClassName) && info.IsEnabled) return button;
        }
        return null;
    }

    // Returns (invoked, alreadyOpen). A menu that is already open is never
    // toggled again, so a second press cannot close what the first opened.
    private static (bool Invoked, bool AlreadyOpen) TryInvokeStartButton()
    {
        // Two attempts: an automation exception in the first leads to one fresh search.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var button = FindStartButtonElement();
                if (button is null) return (false, false);
                // The taskbar's process is allowed to set the foreground before the button is
                // pressed; a zero window handle or process id skips this.
                var taskbar = TaskbarNativeMethods.FindWindowW("Shell_TrayWnd", null);
                if (taskbar != nint.Zero)
                {
                    _ = DockNativeMethods.GetWindowThreadProcessId(taskbar, out var taskbarProcess);
                    // Let the taskbar's process bring the Start surface to the foreground.
                    if (taskbarProcess != 0) _ = DockNativeMethods.AllowSetForegroundWindow(taskbarProcess);
                }
                // The toggle pattern is preferred because its state shows an already open Start;
                // with the invoke pattern only the foreground check guards against a second press.
                if (button.TryGetCurrentPattern(TogglePattern.Pattern, out var togglePattern) && togglePattern is TogglePattern toggle)
                {
                    if (toggle.Current.ToggleState == ToggleState.On
                        || ShellSurfaceNativeMethods.IsStartMenuForeground()) return (false, true);
                    toggle.Toggle();
                    return (true, false);
                }
                if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) && pattern is InvokePattern invoke)
                {
                    if (ShellSurfaceNativeMethods.IsStartMenuForeground()) return (false, true);
                    invoke.Invoke();
                    return (true, false);
                }
                return (false, false);
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or ElementNotEnabledException
                                             or InvalidOperationException or COMException)
            {
            }
        }

        return (false, false);
    }

    /// <summary>
    /// Any lookup or pattern failure counts as not toggled.
    /// </summary>
    private static bool IsStartButtonToggledOn()
    {
        try
        {
            var button = FindStartButtonElement();
            return button is not null
                && button.TryGetCurrentPattern(TogglePattern.Pattern, out var pattern) && pattern is TogglePattern toggle
                && toggle.Current.ToggleState == ToggleState.On;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException) { return false; }
    }

    /// <summary>
    /// matches receives automation id, class name and name. Buttons that fail it, are disabled, or
    /// lack the invoke pattern are passed over, and the first remaining one is used.
    /// </summary>
    private static bool TryInvokeTrayButton(Func<string?, string?, string?, bool> matches, Func<bool>? stillWanted = null)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // Tray elements change often; re-resolve them on every attempt.
                var tray = AutomationElement.RootElement.FindFirst(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ClassNameProperty, "Shell_TrayWnd"));
                if (tray is null) return false;

                foreach (AutomationElement button in tray.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
                {
                    if (!matches(button.Current.AutomationId, button.Current.ClassName, button.Current.Name)) continue;
                    if (!button.Current.IsEnabled) continue;
                    if (!button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) || pattern is not InvokePattern invoke) continue;
                    // When stillWanted says the surface is no longer needed, the press is skipped
                    // but true is returned, so callers treat the request as handled.
                    if (stillWanted is not null && !stillWanted()) return true;   // a competing activation
                    invoke.Invoke();
                    return true;
                }
                return false;
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or ElementNotEnabledException
                                             or InvalidOperationException or COMException)
            {
                // Tray content changed between query and invocation; search once more.
            }
        }

        return false;
    }

    /// <summary>
    /// Shell-executes the URI and returns true whenever Process.Start did not throw; any returned
    /// process object is disposed at once.
    /// </summary>
    private static bool OpenSettings(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
