namespace NorroTia.Core.Dock;

public static class WindowActivationRules
{
    /// <summary>
    /// Walks the owner/popup chain starting at <paramref name="candidate"/>; true when the window or an
    /// owned popup (menu/dialog/flyout raised above the registered window) is currently the foreground.
    /// </summary>
    public static bool IsWindowOrOwnedPopup(nint window, nint candidate, Func<nint, nint> readOwner)
    {
        // Follows the owner chain at most 8 hops from the candidate, so an owner cycle cannot spin
        // forever. A zero owner ends the walk. For example, popup → dialog → window matches on the
        // third check, at depth 2.
        for (var depth = 0; depth < MaxOwnerChainDepth && candidate != 0; candidate = readOwner(candidate), depth++)
        {
            if (candidate == window)
            {
                return true;
            }
        }

        return false;
    }

    private const int MaxOwnerChainDepth = 8;

    /// <summary>
    /// A deferred foreground retry is only legitimate while the last-input tick snapshotted at request time
    /// is still current, and the foreground root is unchanged, unresolved, or already the target root.
    /// </summary>
    public static bool CanRetryForegroundRequest(
        nint originalForegroundRoot,
        nint currentForegroundRoot,
        uint? inputTickAtRequest,
        uint? currentInputTick,
        nint targetRoot = 0)
    {
        // A null snapshot never allows a retry. Any input tick newer than the snapshot also
        // cancels it, because the user has acted since the request.
        if (inputTickAtRequest == null || inputTickAtRequest != currentInputTick)
        {
            return false;
        }

        // A zero current root means the foreground could not be resolved, and it is treated as
        // unchanged rather than as a switch.
        var foregroundUnchanged = currentForegroundRoot == 0 || currentForegroundRoot == originalForegroundRoot;
        // With targetRoot left at zero, only the unchanged case passes.
        return foregroundUnchanged || (targetRoot != 0 && currentForegroundRoot == targetRoot);
    }

    /// <summary>
    /// Resolves the window a grouped activation should surface: the deepest still-eligible window in the
    /// rootOwner's owner+popup chain (the last activated popup within that owner subtree), falling back to
    /// the first eligible window owned by the same root owner (a RootOwner view, not every window that
    /// merely shares a process), then the root itself. Ineligible chain entries are skipped, never returned.
    /// </summary>
    public static nint ResolveRepresentativeWindow(
        nint rootOwner,
        Func<nint, nint> getLastActivePopup,
        Func<nint, bool> isEligible,
        IReadOnlyList<nint>? fallbackEligibleInRootOwner = null)
    {
        ArgumentNullException.ThrowIfNull(getLastActivePopup);
        ArgumentNullException.ThrowIfNull(isEligible);

        if (rootOwner == 0)
        {
            return 0;
        }

        var current = rootOwner;
        // The root is the chain result only when no popup beyond it turns out to be eligible.
        var chainEligible = isEligible(rootOwner) ? rootOwner : 0;
        var visited = new HashSet<nint> { rootOwner };
        for (var depth = 0; depth < MaxPopupChainDepth; depth++)
        {
            var next = getLastActivePopup(current);
            // Stops on a null popup, a window that names itself as its own popup, or a handle
            // already seen. The visited set stops an A→B→A cycle from being walked until the depth
            // cap.
            if (next == 0 || next == current || !visited.Add(next))
            {
                break;
            }

            current = next;
            // Ineligible popups are passed over but become the next hop. The walk ends at the
            // first eligible popup found beyond the root.
            if (isEligible(next))
            {
                chainEligible = next;
                break;
            }
        }

        if (chainEligible != 0)
        {
            return chainEligible;
        }

        if (fallbackEligibleInRootOwner != null)
        {
            foreach (var candidate in fallbackEligibleInRootOwner)
            {
                if (candidate != 0 && isEligible(candidate))
                {
                    return candidate;
                }
            }
        }

        // The root is returned even when it is ineligible, so a non-zero root never yields zero.
        return rootOwner;
    }

    private const int MaxPopupChainDepth = 16;

    /// <summary>
    /// Decides whether a visible top-level window belongs in the Dock. Non-app tool/no-activate windows never
    /// qualify. A cloaked window is a hidden window on another desktop and is never Dock-visible; otherwise app
    /// windows always qualify. For non-cloaked classic windows we keep real document/browser/IDE windows, which
    /// commonly report IsWindowDisabled while still eligible for the Dock as long as they have a title.
    /// Disabled modal/menu shells with no title (e.g. a disabled Shell_TrayWnd or GhostWindow) must be filtered out.
    /// Tiny windows (width or height <= 1, typically locked pin helpers) are filtered out too.
    /// </summary>
    public static bool ShouldIncludeTopLevelWindow(
        bool isAppWindow,
        bool isToolWindow,
        bool isNoActivate,
        bool isCloaked,
        bool isMinimized,
        bool isLayeredClickThrough,
        bool isDisabled,
        bool hasTitle,
        int width,
        int height)
    {
        // The app-window flag overrides the tool and no-activate styles.
        if (!isAppWindow && (isToolWindow || isNoActivate))
        {
            return false;
        }

        // Checked before the app-window shortcut, so a cloaked app window is still excluded.
        if (isCloaked)
        {
            return false;
        }

        if (isAppWindow)
        {
            return true;
        }

        // Minimized non-app windows skip the size, click-through and disabled checks and always
        // qualify.
        if (!isMinimized)
        {
            if (width <= 1 || height <= 1)
            {
                return false;
            }

            // Fully click-through overlays should stay hidden.
            if (isLayeredClickThrough)
            {
                return false;
            }

            // A regular disabled dialog/owned window is still reported and must survive the same
            // titled-window filter used by non-app owned windows.
            if (isDisabled && !hasTitle)
            {
                return false;
            }
        }

        return true;
    }

    public static WindowCandidateInfo? SelectActivationTarget(
        IReadOnlyList<WindowCandidateInfo> liveWindows,
        Func<nint, int>? attentionPriority = null,
        nint preferredMinimizedHandle = 0)
    {
        ArgumentNullException.ThrowIfNull(liveWindows);

        if (liveWindows.Count == 0)
        {
            return null;
        }

        // Pending notifications outrank the one-click MRU switch model: when any directly activatable
        // live window has pending attention, activation targets the highest-priority such window.
        if (attentionPriority != null)
        {
            // Never let a pending-attention pick target a window we cannot direct-activate. Filter to
            // direct-activatable windows, then prefer attention-flashing handles before falling back.
            var directlyActivatable = liveWindows.Where(w => w.CanActivateDirectly).ToArray();
            // If no window can be activated directly, attention is ignored and the normal MRU pick
            // applies.
            if (directlyActivatable.Length > 0)
            {
                // Priority 2 or higher outranks priority 1. Values below 1 count as no pending
                // attention.
                var attentionFlashing = directlyActivatable
                    .Where(w => attentionPriority(w.Handle) >= 2)
                    .ToArray();
                if (attentionFlashing.Length > 0)
                {
                    return PickPreferredCandidate(attentionFlashing, preferredMinimizedHandle);
                }

                var pendingAttention = directlyActivatable
                    .Where(w => attentionPriority(w.Handle) >= 1)
                    .ToArray();
                if (pendingAttention.Length > 0)
                {
                    return PickPreferredCandidate(pendingAttention, preferredMinimizedHandle);
                }
            }
        }

        return PickPreferredCandidate(liveWindows, preferredMinimizedHandle);
    }

    /// <summary>
    /// Order of preference: restored titled; preferred minimized titled; any restored; preferred
    /// minimized untitled; any minimized titled; any minimized; then the first candidate. Callers
    /// must pass a non-empty list, because the last step indexes [0].
    /// </summary>
    private static WindowCandidateInfo PickPreferredCandidate(IReadOnlyList<WindowCandidateInfo> candidates, nint preferredMinimizedHandle = 0)
    {
        // Prefer a normal restored titled window so a frameless neighbor cannot win just by appearing earlier.
        var normalTitled = candidates.FirstOrDefault(w => !w.IsMinimized && w.CanActivateDirectly && w.HasTitle);
        if (normalTitled != null)
        {
            return normalTitled;
        }

        // Before accepting a frameless/non-minimized fallback, honor the known MRU handle if it is minimized
        // and target-activatable. This keeps clean-launch minimized recall deterministic without letting a
        // non-minimized frameless helper win when the tile member is intentionally untitled or no longer live MRU.
        var preferredMinimizedFallback = preferredMinimizedHandle == 0
            ? null
            : candidates.FirstOrDefault(w =>
                w.Handle == preferredMinimizedHandle && w.IsMinimized && w.CanActivateDirectly && w.HasTitle);
        if (preferredMinimizedFallback != null)
        {
            return preferredMinimizedFallback;
        }

        var nonMinimized = candidates.FirstOrDefault(w => !w.IsMinimized && w.CanActivateDirectly);
        if (nonMinimized != null)
        {
            return nonMinimized;
        }

        var preferredMinimizedUntitled = preferredMinimizedHandle == 0
            ? null
            : candidates.FirstOrDefault(w =>
                w.Handle == preferredMinimizedHandle && w.IsMinimized && w.CanActivateDirectly);
        if (preferredMinimizedUntitled != null)
        {
            return preferredMinimizedUntitled;
        }

        var minimizedTitled = candidates.FirstOrDefault(w => w.IsMinimized && w.CanActivateDirectly && w.HasTitle);
        // The final [0] fallback can return a window that cannot be activated directly.
        return minimizedTitled ?? candidates.FirstOrDefault(w => w.IsMinimized && w.CanActivateDirectly)! ?? candidates[0];
    }

    /// <summary>Builds the user-facing reason when Windows blocks setting a foreground window.</summary>
    public static string FormatSwitchBlockedMessage(string displayName, bool targetElevated, bool foregroundElevated)
        => FormatSwitchBlockedMessage(
            displayName,
            targetElevated ? WindowElevationStatus.Elevated : WindowElevationStatus.Limited,
            foregroundElevated ? WindowElevationStatus.Elevated : WindowElevationStatus.Limited);

    /// <summary>
    /// The bool overload only ever passes Elevated or Limited, so the Unknown branches are reached
    /// only through this signature.
    /// </summary>
    public static string FormatSwitchBlockedMessage(
        string displayName,
        WindowElevationStatus targetElevation,
        WindowElevationStatus foregroundElevation,
        bool stillMinimized = false)
    {
        // A blank or whitespace name falls back to a generic app label.
        var name = string.IsNullOrWhiteSpace(displayName) ? "该应用" : displayName;
        // Target elevation is checked first, so an elevated or unreadable target decides the
        // message whatever the foreground is.
        if (targetElevation == WindowElevationStatus.Elevated)
        {
            // The minimized variants send the user to the native taskbar or Alt+Tab instead.
            return stillMinimized
                ? name + " 正在以管理员身份运行，Windows 不允许普通权限的 Dock 还原它，请从原生任务栏或按 Alt+Tab 切换。"
                : name + " 正在以管理员身份运行，Windows 不允许普通权限的 Dock 切换它。";
        }

        if (targetElevation == WindowElevationStatus.Unknown)
        {
            return stillMinimized
                ? "无法读取 " + name + " 的权限（可能以管理员运行或受系统保护），Dock 无法直接还原它，请从原生任务栏或按 Alt+Tab 切换。"
                : "无法读取 " + name + " 的权限（可能以管理员运行或受系统保护），Windows 阻止了 Dock 切换它。";
        }

        return foregroundElevation == WindowElevationStatus.Elevated
            ? (stillMinimized
                ? "当前前台是管理员程序，Windows 阻止了还原 " + name + "，请从原生任务栏或按 Alt+Tab 切换。"
                : "当前前台是管理员程序，Windows 阻止了切换到 " + name + "，已闪烁提醒")
            : foregroundElevation == WindowElevationStatus.Unknown
                ? (stillMinimized
                    ? "当前前台受系统权限保护，Windows 阻止了还原 " + name + "，请从原生任务栏或按 Alt+Tab 切换。"
                    : "当前前台受系统权限保护，Windows 阻止了切换到 " + name + "，已闪烁提醒")
                : stillMinimized
                    ? "Windows 阻止了还原 " + name + "，请从原生任务栏或按 Alt+Tab 切换。"
                    : "Windows 阻止了切换到 " + name + "，已闪烁提醒";
    }

    public static string FormatMinimizeBlockedMessage(string displayName, WindowElevationStatus targetElevation)
    {
        var name = string.IsNullOrWhiteSpace(displayName) ? "该应用" : displayName;
        // Any status other than Elevated or Unknown gets the plain message.
        return targetElevation switch
        {
            WindowElevationStatus.Elevated =>
                name + " 以管理员权限运行，Dock 无法最小化它。请使用该窗口的最小化按钮。",
            WindowElevationStatus.Unknown =>
                "无法读取 " + name + " 的权限（可能以管理员运行或受系统保护），Dock 无法最小化它。请使用该窗口的最小化按钮。",
            _ => "Dock 无法最小化 " + name + "。请使用该窗口的最小化按钮。"
        };
    }

    /// <summary>
    /// Taskbar elevation outranks foreground elevation. If neither is elevated, the generic retry
    /// message is used.
    /// </summary>
    public static string FormatStartMenuBlockedMessage(bool taskbarElevated, bool foregroundElevated)
        => taskbarElevated
            ? "Windows 资源管理器正在以管理员身份运行，普通权限的 Dock 无法打开开始菜单，请按键盘 Win 键。"
            : foregroundElevated
                ? "当前前台是管理员程序，Windows 阻止了打开开始菜单。请先切换到其他窗口或按键盘 Win 键。"
                : "无法打开 Windows 开始菜单，请稍后重试。";
}

/// <summary>
/// A window tracked by the Dock.
/// </summary>
public sealed record TrackedWindow(
    nint Handle,
    uint ProcessId,
    string Title,
    string AppUserModelId,
    string ExecutablePath,
    bool IsForeground,
    bool IsMinimized);

/// <summary>
/// A group of windows that belong to the same application.
/// </summary>
public sealed record WindowGroup(
    string Key,
    string DisplayName,
    IReadOnlyList<TrackedWindow> Windows);
