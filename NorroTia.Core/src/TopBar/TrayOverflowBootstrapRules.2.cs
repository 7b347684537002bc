/*
 * Decides whether to read the tray overflow area, offer a manual retry, or do nothing, based on
 * the Explorer process, chevron state, read errors and icons not yet synced. Small predicates
 * decide when a retry shows and whether focus may return to the panel.
 */
namespace NorroTia.Core.TopBar;

public readonly record struct TrayExplorerInstance(uint ProcessId, long? StartedUtcTicks);

public static class TrayOverflowBootstrapRules
{
    public static TrayOverflowBootstrapDecision Decide(
        TrayExplorerInstance explorer,
        bool hasReadableOverflow,
        bool? hasChevron,
        TrayExplorerInstance? lastAttempt,
        bool manualRetry,
        bool hasOverflowReadError = false,
        bool taskbarHidden = false,
        bool hasNewUnmatchedRegisteredIcons = false)
    {
        // If the overflow is already readable and no new unmatched icons exist, nothing needs
        // doing.
        if (hasReadableOverflow && !hasNewUnmatchedRegisteredIcons) return TrayOverflowBootstrapDecision.Skip;
        // With no Explorer process, only a manual request, a read error or an unknown chevron
        // state offers a retry.
        if (explorer.ProcessId == 0) return manualRetry || hasOverflowReadError || hasChevron is null
            ? TrayOverflowBootstrapDecision.OfferRetry
            : TrayOverflowBootstrapDecision.Skip;
        // This counts as a repeat of the last attempt when the process ID matches and the start
        // times are equal, or when either start time is unknown.
        var sameAttempt = lastAttempt is { } attempt &&
            attempt.ProcessId == explorer.ProcessId &&
            (attempt.StartedUtcTicks is null ||
                explorer.StartedUtcTicks is null ||
                attempt.StartedUtcTicks == explorer.StartedUtcTicks);
        if (hasChevron == false) return manualRetry || hasOverflowReadError ? TrayOverflowBootstrapDecision.OfferRetry : TrayOverflowBootstrapDecision.Skip;
        // With the taskbar hidden, only a manual request leads to an attempt.
        if (taskbarHidden) return manualRetry ? TrayOverflowBootstrapDecision.Attempt : TrayOverflowBootstrapDecision.OfferRetry;
        // Automatic attempts are not repeated against the same Explorer instance unless new
        // unmatched icons have appeared.
        return hasChevron is null ||
               (!manualRetry && sameAttempt && !hasNewUnmatchedRegisteredIcons)
            ? TrayOverflowBootstrapDecision.OfferRetry
            : TrayOverflowBootstrapDecision.Attempt;
    }

    public static bool HasNewUnmatchedRegisteredIcons(IReadOnlyCollection<string> currentUnmatched, IReadOnlySet<string>? syncedKeys)
    {
        if (currentUnmatched.Count == 0) return false;
        // With no synced set, any unmatched key counts as new.
        if (syncedKeys is null || syncedKeys.Count == 0) return true;
        foreach (var key in currentUnmatched)
            if (!syncedKeys.Contains(key)) return true;
        return false;
    }

    public static bool ShowsRetryWithoutSync(
        bool hasReadableOverflow,
        bool taskbarHidden,
        bool hasNewUnmatchedRegisteredIcons)
    {
        return !hasReadableOverflow || (taskbarHidden && hasNewUnmatchedRegisteredIcons);
    }

    public static bool IsOverflowReadable(bool hasSurface, bool hasReadError) => hasSurface && !hasReadError;

    public static bool NeedsRetry(bool nativeOverflowClosed, bool readSameExplorer, bool hasReadableOverflow)
        => !nativeOverflowClosed || !readSameExplorer || !hasReadableOverflow;

    /// <summary>
    /// Focus returns only to a real panel when the user has not switched away, and only if the
    /// panel or the shell holds focus.
    /// </summary>
    public static bool CanRestoreFocus(nint panel, nint foreground, bool shellHasFocus, bool userSwitchedAway)
        => panel != 0 && !userSwitchedAway &&
           (foreground == panel || shellHasFocus);
}
