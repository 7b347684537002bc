namespace NorroTia.Core.TopBar;

public readonly record struct TrayExplorerInstance(uint ProcessId, long? StartedUtcTicks)
{
    public uint ProcessId { get; init; } = ProcessId;

    /// <summary>Process creation time; PID alone can be reused and must never be a reliable Explorer identity.</summary>
    public long? StartedUtcTicks { get; init; } = StartedUtcTicks;
}

/// <summary>Pure decision rules for first tray refresh vs Explorer overflow visit.</summary>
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
        // A readable overflow with no new unmatched icons always skips, whatever the other inputs
        // are.
        if (hasReadableOverflow && !hasNewUnmatchedRegisteredIcons) return TrayOverflowBootstrapDecision.Skip;
        // An unknown Explorer (PID 0) is never attempted. It skips only on an automatic pass with
        // no read error and a known chevron state.
        if (explorer.ProcessId == 0)
        {
            return !manualRetry && !hasOverflowReadError && hasChevron.HasValue
                ? TrayOverflowBootstrapDecision.Skip
                : TrayOverflowBootstrapDecision.OfferRetry;
        }

        // A missing start time on either side counts as the same Explorer, so only the PID is
        // compared.
        var sameExplorer = lastAttempt is { } tried
            && tried.ProcessId == explorer.ProcessId
            && (tried.StartedUtcTicks is null
                || explorer.StartedUtcTicks is null
                || tried.StartedUtcTicks == explorer.StartedUtcTicks);
        // With no chevron there is no overflow to visit.
        if (hasChevron == false)
        {
            return manualRetry || hasOverflowReadError ? TrayOverflowBootstrapDecision.OfferRetry : TrayOverflowBootstrapDecision.Skip;
        }
        // With the taskbar hidden, only a manual retry attempts the visit.
        if (taskbarHidden) return manualRetry ? TrayOverflowBootstrapDecision.Attempt : TrayOverflowBootstrapDecision.OfferRetry;
        if (!hasChevron.HasValue) return TrayOverflowBootstrapDecision.OfferRetry;
        // An automatic pass does not revisit the same Explorer unless new unmatched icons have
        // appeared.
        return !manualRetry && sameExplorer && !hasNewUnmatchedRegisteredIcons
            ? TrayOverflowBootstrapDecision.OfferRetry
            : TrayOverflowBootstrapDecision.Attempt;
    }

    public static bool HasNewUnmatchedRegisteredIcons(IReadOnlyCollection<string> currentUnmatched, IReadOnlySet<string>? syncedKeys)
    {
        if (currentUnmatched.Count == 0) return false;
        // With nothing synced yet, any unmatched icon counts as new.
        if (syncedKeys is null || syncedKeys.Count == 0) return true;

        foreach (var key in currentUnmatched)
        {
            if (!syncedKeys.Contains(key)) return true;
        }
        return false;
    }

    /// <summary>Whether the floating tray should show Retry instead of recommendations when sync fails.</summary>
    public static bool ShowsRetryWithoutSync(bool hasReadableOverflow, bool taskbarHidden, bool hasNewUnmatchedRegisteredIcons)
        => !hasReadableOverflow || (taskbarHidden && hasNewUnmatchedRegisteredIcons);

    public static bool IsOverflowReadable(bool hasSurface, bool hasReadError) => hasSurface && !hasReadError;

    /// <summary>
    /// Any one failed condition is enough to need a retry.
    /// </summary>
    public static bool NeedsRetry(bool nativeOverflowClosed, bool readSameExplorer, bool hasReadableOverflow)
        => !nativeOverflowClosed || !readSameExplorer || !hasReadableOverflow;

    /// <summary>
    /// The Explorer overflow panel is transient, while NorroTia's floating panel is expected to remain usable. Do not
    /// steal focus from a different application after the panel changes state asynchronously.
    /// </summary>
    public static bool CanRestoreFocus(nint panel, nint foreground, bool shellHasFocus, bool userSwitchedAway)
        => panel != nint.Zero && !userSwitchedAway && (foreground == panel || shellHasFocus);
}
